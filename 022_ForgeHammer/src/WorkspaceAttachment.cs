/*
 * Holds UI-facing state for a file attached to a workspace, with observable status and record. It
 * also defines an AI provider wrapper that can send reasoning to a local Codex profile through the
 * same router, and a record for pairing token data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.AI.Abstractions;
using Forge.AI.Anthropic;
using Forge.AI.Codex;
using Forge.AI.OpenAI;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class WorkspaceAttachment(string localPath, string fileName, long length, EngineeringAttachmentClassification classification, bool preserveAsProjectArtifact, bool deleteLocalFileAfterUpload = false) : ObservableObject
{
    public string LocalPath { get; } = localPath;
    public string FileName { get; } = fileName;
    public long Length { get; } = length;
    /// <summary>
    /// 1536 bytes shows "1.5 KB" and 1048576 bytes shows "1.0 MB", formatted with the current
    /// culture.
    /// </summary>
    public string SizeDisplay => Length >= 1024 * 1024 ? $"{Length / 1024d / 1024d:N1} MB" : $"{Length / 1024d:N1} KB";
    public EngineeringAttachmentClassification Classification { get; } = classification;
    public bool PreserveAsProjectArtifact { get; } = preserveAsProjectArtifact;
    public bool DeleteLocalFileAfterUpload { get; } = deleteLocalFileAfterUpload;
    /// <summary>
    /// The toolkit's source generator turns these fields into Status and Record properties that
    /// raise change notifications.
    /// </summary>
    [ObservableProperty] private string _status = "READY FOR GO";
    [ObservableProperty] private EngineeringAttachmentRecord? _record;
}

public sealed class SelectableAIProvider(IAIProvider router) : IAIProvider
{
    /// <summary>
    /// The flag is read on every Name and ReasonAsync call, so toggling it affects the next
    /// request.
    /// </summary>
    public bool UseLocalCodex { get; set; }
    public string Name => UseLocalCodex ? "Codex" : router.Name;
    public Task<AIReasoningResult> ReasonAsync(AIExecutionContext context, CancellationToken cancellationToken = default)
    {
        // In local mode, a copy of the context is sent with profile "Codex", model "default" and
        // an empty secret reference. Otherwise the context is passed on unchanged.
        var routed = UseLocalCodex
            ? context with { ProviderProfile = "Codex", Model = "default", SecretReference = string.Empty }
            : context;
        return router.ReasonAsync(routed, cancellationToken);
    }
}

public sealed record HammerPairingToken(int Version, string AnvilUrl, Guid OrganizationId, string InvitationCode, string CertificateSha256, DateTimeOffset ExpiresAt);
