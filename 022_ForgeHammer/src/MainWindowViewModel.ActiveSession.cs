/*
 * Drives the checked-out engineer session that is currently selected: checking it in, opening its
 * development or production site, answering approval requests, timing Director work, assigning
 * missions and staging evidence files. Most project actions do no work here; they write a
 * Directive on the selected session and hand it to DirectWorkAsync. IsBusy guards check-in,
 * mission assignment and attachment changes against overlapping runs, and StatusMessage carries
 * the outcome or the caught exception text back to the window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.EngineerRegistry.Abstractions;
using Forge.AI.Abstractions;
using Forge.AI.Anthropic;
using Forge.AI.Codex;
using Forge.AI.OpenAI;
using Forge.Domain;
using Forge.Messaging.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Microsoft.Win32;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable, ICodexExecutionToolHost
{
    [RelayCommand]
    private async Task CheckInAsync()
    {
        // Keep a local reference, because the selection is replaced after the session is removed
        // from ActiveSessions but the message and refresh below still need it.
        var active = SelectedActiveSession;
        if (active is null || IsBusy) return;
        IsBusy = true;
        try
        {
            // Stop the timer before reading DirectorMinutes so the reported human time is fixed at
            // check-in.
            active.StopDirectorTimer();
            var humanMinutes = active.DirectorMinutes;
            // Only records from GetRecentAsync with a limit of 200 are considered, and of those
            // only the ones that started at or after this session began are kept.
            var telemetry = (await active.Connection.Stores.GetRecentAsync(active.Engineer.EngineerId, 200)).Where(item => item.StartedAt >= active.Session.StartedAt).ToArray();
            // Token counts are summed over the kept records; for example, records with 120 and 80
            // input tokens report 200. Completion runs before check-in, so if it throws, the
            // session stays in the list and is not checked in.
            var completion = await active.Connection.Client.CompleteEngineeringSessionAsync(
                active.Session,
                humanMinutes,
                telemetry.Sum(item => item.InputTokens),
                telemetry.Sum(item => item.OutputTokens),
                0m,
                $"Hammer checkout session completed.");
            await active.Connection.Client.CheckInAsync(active.Checkout, _clientId, _clientName);
            ActiveSessions.Remove(active);
            // Falls back to the first remaining session, or null when none is left.
            SelectedActiveSession = ActiveSessions.FirstOrDefault();
            StatusMessage = $"{active.Engineer.DisplayName} checked in. Anvil recorded session {completion.Session.SessionId:D} and {completion.Billing.BillingModel} billing ({completion.Billing.BillableAmount:C}).";
            // Refresh only when the visible connection is the one this session came from.
            if (ReferenceEquals(SelectedConnection, active.Connection)) await RefreshAsync();
        }
        catch (Exception exception) { StatusMessage = exception.Message; }
        finally { IsBusy = false; NotifyState(); }
    }


    [RelayCommand]
    private async Task TestDevelopmentAsync()
    {
        // OpenProjectTargetAsync reports failures by throwing, and they become the status text
        // here.
        try { await OpenProjectTargetAsync(production: false); }
        catch (Exception exception) { StatusMessage = "Forge could not open the development site: " + exception.Message; }
    }

    [RelayCommand]
    private Task PromoteToProductionAsync()
    {
        // Promotion is requested as a directive to the engineer through RunProjectActionAsync, not
        // performed by Hammer itself.
        return RunProjectActionAsync(
            "Promote to Production",
            "Using the existing approved commit IDs and artifact checksums, prepare the configured production promotion through the appropriate Spark. Confirm the exact production target and request explicit Director approval before any externally visible change. Record deployment and rollback evidence.");
    }

    [RelayCommand]
    private async Task TestProductionAsync()
    {
        try { await OpenProjectTargetAsync(production: true); }
        catch (Exception exception) { StatusMessage = "Forge could not open the production site: " + exception.Message; }
    }

    private async Task OpenProjectTargetAsync(bool production)
    {
        // Throws rather than setting status, so the calling command adds its own prefix to the
        // message.
        var active = SelectedActiveSession ?? throw new InvalidOperationException("Check out a Product Engineer first.");
        if (active.Connection.Harness is not IWorkspaceActionHarness action)
            throw new InvalidOperationException("The selected access mode cannot inspect the development project.");
        // The status action name is chosen by target kind, and the URL is then searched for in
        // both the summary and the output.
        var status = await action.ExecuteWorkspaceActionAsync(active.Session, production ? "view_production_status" : "view_development_status", CancellationToken.None);
        var url = DeploymentTargetHelper.TryExtractAbsoluteUrl(status.Summary + "\n" + status.Output);
        if (url is null)
            throw new InvalidOperationException("No approved target URL was reported for this project.");
        // Each kind of URL must pass its own address check, so a development address is never
        // opened as production or the reverse.
        if (production && !DeploymentTargetHelper.LooksProduction(url))
            throw new InvalidOperationException("The reported production URL did not look like a production address; Forge did not open it.");
        if (!production && !DeploymentTargetHelper.LooksDevelopment(url))
            throw new InvalidOperationException("The reported development URL did not look like a development address; Forge did not open it.");
        Navigate(url);
        StatusMessage = (production ? "Production" : "Development") + " target opened: " + url;
    }

    /// <summary>Opens a checked web address in the default browser.</summary>
    private static void Navigate(string url)
    {
        // TryGetWebAddress must yield a URI before anything is launched, and only its AbsoluteUri
        // is passed on.
        if (!TryGetWebAddress(url, out var uri))
            throw new InvalidOperationException("Only an absolute http or https address can be opened.");
        // UseShellExecute lets the operating system give the address to the default browser
        // instead of starting it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task ApproveRequestedActionAsync()
    {
        var active = SelectedActiveSession;
        // Does nothing when no request is pending, so a second click after a reply has no effect.
        if (active is null || !active.ApprovalRequired) return;
        var request = active.ApprovalRequest;
        // The request text is copied first, then the pending state is cleared before work resumes,
        // so the same request is not answered twice.
        active.ApprovalRequired = false;
        active.ApprovalRequest = string.Empty;
        active.Directive = "Approved. Proceed with the requested action exactly as described: " + request;
        await DirectWorkAsync();
    }

    [RelayCommand]
    private async Task RejectRequestedActionAsync()
    {
        var active = SelectedActiveSession;
        if (active is null || !active.ApprovalRequired) return;
        var request = active.ApprovalRequest;
        active.ApprovalRequired = false;
        active.ApprovalRequest = string.Empty;
        // Works like approval but tells the engineer to go on without the action or report what
        // blocks it.
        active.Directive = "Rejected. Do not perform the requested action. Continue safely without it, or report the concrete blocker: " + request;
        await DirectWorkAsync();
    }

    private async Task RunProjectActionAsync(string title, string instruction)
    {
        if (SelectedActiveSession is null)
        {
            StatusMessage = "Check out a Product Engineer first.";
            return;
        }
        // Overwrites any Directive the user had typed, since DirectWorkAsync sends this text.
        SelectedActiveSession.Directive = title + ". " + instruction;
        await DirectWorkAsync();
    }


    [RelayCommand]
    private void StartDirectorTimer()
    {
        // The timer commands return silently with no session; Director time is tracked apart from
        // checkout time.
        if (SelectedActiveSession is null) return;
        SelectedActiveSession.StartDirectorTimer();
        StatusMessage = "Director work timer started for " + SelectedActiveSession.Engineer.DisplayName + ". Checkout time remains separate.";
    }

    [RelayCommand]
    private void PauseDirectorTimer()
    {
        if (SelectedActiveSession is null) return;
        SelectedActiveSession.PauseDirectorTimer();
        StatusMessage = "Director work timer paused at " + SelectedActiveSession.DirectorTimeDisplay + ". AI and Spark usage continue independently.";
    }

    [RelayCommand]
    private void StopDirectorTimer()
    {
        if (SelectedActiveSession is null) return;
        SelectedActiveSession.StopDirectorTimer();
        StatusMessage = "Director work timer stopped at " + SelectedActiveSession.DirectorTimeDisplay + ".";
    }

    [RelayCommand]
    private async Task AssignMissionAsync()
    {
        var active = SelectedActiveSession;
        if (active is null || IsBusy) return;
        // Both fields must hold non-whitespace text; acceptance criteria may be empty.
        if (string.IsNullOrWhiteSpace(MissionTitle) || string.IsNullOrWhiteSpace(MissionObjective))
        {
            StatusMessage = "Enter a mission title and objective.";
            return;
        }
        IsBusy = true;
        try
        {
            // Splitting on both CR and LF with empty entries removed handles CRLF text; for
            // example, "Fast\r\n  Tested\r\n" gives "Fast" and "Tested".
            var criteria = AcceptanceCriteria.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The kernel must implement IEngineeringOperationsService; if it does not, the cast
            // throws and the message is shown as status.
            var mission = await ((IEngineeringOperationsService)active.Connection.Kernel).AssignMissionAsync(new MissionAssignment(
                active.Connection.Session.OrganizationId,
                active.Engineer.EngineerId,
                active.Engineer.ProductOwnership,
                MissionTitle.Trim(),
                MissionPriority.Normal,
                MissionObjective.Trim(),
                criteria));
            // Inputs are cleared only after a successful assignment, so a failure keeps what the
            // user typed.
            MissionTitle = string.Empty;
            MissionObjective = string.Empty;
            AcceptanceCriteria = string.Empty;
            // Reloads the workspace focused on the new mission id.
            await LoadWorkspaceAsync(active, mission.MissionId);
            StatusMessage = $"Mission assigned to {active.Engineer.DisplayName}; Anvil recorded the mission, timeline, journal, intelligence, and rebuilt memory.";
        }
        catch (Exception exception) { StatusMessage = exception.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void AttachFiles()
    {
        var active = SelectedActiveSession;
        if (active is null || IsBusy) return;
        var dialog = new OpenFileDialog { Title = $"Attach mission evidence for {active.Engineer.DisplayName}", Multiselect = true, CheckFileExists = true, Filter = "Supported evidence|*.xlsx;*.xls;*.csv;*.tsv;*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf;*.docx;*.txt;*.json;*.log;*.zip|All files|*.*" };
        if (dialog.ShowDialog() is not true) return;
        foreach (var path in dialog.FileNames)
        {
            var info = new FileInfo(path);
            // Empty files and files over AnvilAttachmentStoreMaximumBytes are skipped, and the
            // remaining selected files are still processed.
            if (info.Length == 0 || info.Length > AnvilAttachmentStoreMaximumBytes)
            {
                StatusMessage = $"{info.Name} was not attached. Files must be between 1 byte and 20 MB.";
                continue;
            }
            // Paths are compared ignoring case, so choosing the same file again does not add a
            // duplicate.
            if (!active.Attachments.Any(item => string.Equals(item.LocalPath, path, StringComparison.OrdinalIgnoreCase)))
                active.Attachments.Add(new WorkspaceAttachment(path, info.Name, info.Length, AttachmentClassification, PreserveAttachmentsAsProjectArtifacts, deleteLocalFileAfterUpload: false));
        }
        // The count covers every attachment on the session, including earlier ones; for example,
        // one gives "1 attachment" and three give "3 attachments".
        StatusMessage = $"{active.Attachments.Count} attachment{(active.Attachments.Count == 1 ? string.Empty : "s")} ready. GO will preserve them in Anvil before reasoning begins.";
    }

    public void AttachClipboardImage(string path, string fileName)
    {
        var active = SelectedActiveSession;
        if (active is null || IsBusy)
        {
            // The pasted image is a temporary file, so it is deleted whenever it is not attached.
            TryDeleteTemporaryAttachment(path);
            StatusMessage = "Check out a Product Engineer before pasting a screenshot.";
            return;
        }
        var info = new FileInfo(path);
        // Unlike files picked in the dialog, existence is checked here, because the temporary file
        // may be gone.
        if (!info.Exists || info.Length == 0 || info.Length > AnvilAttachmentStoreMaximumBytes)
        {
            TryDeleteTemporaryAttachment(path);
            StatusMessage = "The screenshot was not attached. Images must be between 1 byte and 20 MB.";
            return;
        }
        // Pasted images are not checked for duplicates and are marked for deletion after upload.
        active.Attachments.Add(new WorkspaceAttachment(path, fileName, info.Length, AttachmentClassification, PreserveAttachmentsAsProjectArtifacts, deleteLocalFileAfterUpload: true));
        StatusMessage = fileName + " pasted and ready. GO will preserve it in Anvil before reasoning begins.";
    }

    public void ReportClipboardAttachmentFailure(string message)
    {
        // Called by the clipboard code when it cannot produce a file to attach.
        StatusMessage = "Hammer could not attach the pasted screenshot: " + message;
    }

    [RelayCommand]
    private void RemoveAttachment(WorkspaceAttachment attachment)
    {
        if (attachment is null || SelectedActiveSession is null || IsBusy) return;
        SelectedActiveSession.Attachments.Remove(attachment);
        // Only temporary pasted files are deleted on removal; files the user chose are left alone.
        if (attachment.DeleteLocalFileAfterUpload) TryDeleteTemporaryAttachment(attachment.LocalPath);
    }

    private static void TryDeleteTemporaryAttachment(string path)
    {
        // Best effort: a missing file or a delete error is ignored so that clean-up never breaks
        // the command.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
